/*
 * Tests the long-term page. Each domain is a MindMapCard: its first control shows a two-digit
 * index and its second the name, whose context menu renames or deletes the domain. A multiline box
 * holds the primary goal and single-line rows hold child goals. The onboarding tip appears on the
 * first start only. Name prompts and delete confirmations are answered from timers queued before
 * the click, and the results are checked on screen and in the saved domains.
 */
namespace WeekTraceV2.Tests;

public class LongTermTests : UiTest
{
    private static List<MindMapCard> Cards(Form form) => All(form).OfType<MindMapCard>().ToList();
    private static string Index(MindMapCard card) => card.Controls[0].Text;
    private static string Name(MindMapCard card) => card.Controls[1].Text;
    private List<string> SavedNames() => Saved().Domains.Select(domain => domain.Name).ToList();

    /// <summary>
    /// A null text presses Cancel. Any other text is typed into the prompt and accepted.
    /// </summary>
    private static void Prompt(string? text) => Answer(dialog => dialog is TextPromptForm, dialog =>
    {
        if (text is null) { ((Button)dialog.CancelButton!).PerformClick(); return; }
        Find<TextBox>(dialog).Text = text;
        ((Button)dialog.AcceptButton!).PerformClick();
    });

    /// <summary>
    /// The message box is matched by its type name, and setting DialogResult closes it with that
    /// answer.
    /// </summary>
    private static void Confirm(DialogResult result) => Answer(dialog => dialog.GetType().Name == "MessageBoxForm", dialog => dialog.DialogResult = result);

    [Fact]
    public void GoalsOfADomainAreEditedAndTheTipShowsOnFirstStartOnly()
    {
        var form = Open("longterm");
        Assert.Equal(["工作", "健身", "阅读"], Cards(form).Select(Name));
        var tip = Find<OnboardingTip>(form);
        Click(tip, "知道了");
        Assert.Empty(All(form).OfType<OnboardingTip>());

        var card = Cards(form)[0];
        // The multiline box is the domain's primary goal. Each child goal added is a single-line
        // box, and the newest one is the last.
        Find<TextBox>(card, box => box.Multiline).Text = "升职";
        Click(card, "＋ 添加子目标");
        Find<TextBox>(card, box => !box.Multiline).Text = "学会演讲";
        Click(card, "＋ 添加子目标");
        All(card).OfType<TextBox>().Last().Text = "带新人";
        WaitSaved(form);
        Assert.Equal("升职", Saved().Domains[0].PrimaryGoal);
        Assert.Equal(["学会演讲", "带新人"], Saved().Domains[0].ChildGoals);

        // Item 0 of a child row's context menu deletes that child goal.
        Find<LinePanel>(card, row => row.Controls.OfType<TextBox>().Any(box => box.Text == "学会演讲")).ContextMenuStrip!.Items[0].PerformClick();
        WaitSaved(form);
        Assert.Equal(["带新人"], Saved().Domains[0].ChildGoals);
        form.Close();

        // A second start on the same data folder shows no tip, so its dismissal is stored.
        Assert.Empty(All(Open("longterm")).OfType<OnboardingTip>());
    }

    [Fact]
    public void ConnectorLinesMeetTheRowsWhileTheGoalsAreScrolled()
    {
        var store = new DataStore(DataFolder);
        var data = store.Load(MainForm.DayKeys);
        // Eight child goals are seeded so that the child viewport has something to scroll.
        data.Domains[0].ChildGoals = ["一", "二", "三", "四", "五", "六", "七", "八"];
        store.Save(data);
        var card = Cards(Open("longterm"))[0];
        var viewport = Field<Panel>(card, "_childViewport");
        viewport.AutoScrollPosition = new Point(0, 30);
        var rows = Field<List<LinePanel>>(card, "_childPanels");
        // After scrolling by 30 px, the first child row sits at -30, so row positions follow the
        // scroll offset.
        Assert.Equal(-30, rows[0].Top);

        using var bitmap = new Bitmap(card.Width, card.Height);
        card.DrawToBitmap(bitmap, new Rectangle(Point.Empty, card.Size));
        // The vertical centre of each row still visible, in card coordinates. The connector must
        // be drawn at these scrolled positions, not the unscrolled ones.
        var centres = rows.Select(row => viewport.Top + row.Top + row.Height / 2).Where(y => y >= viewport.Top && y <= viewport.Bottom).ToList();
        Assert.NotEmpty(centres);
        // 5 px left of the viewport, each visible row centre must be painted in the accent colour.
        foreach (var y in centres) Assert.Equal(Theme.Accent.ToArgb(), bitmap.GetPixel(viewport.Left - 5, y).ToArgb());
    }

    [Fact]
    public void ADomainIsAddedOnlyWithAName()
    {
        var form = Open("longterm");
        Prompt(null);
        Click(form, "＋ 新增领域");
        // A cancelled prompt and a name of only spaces both add no card.
        Prompt("   ");
        Click(form, "＋ 新增领域");
        Assert.Equal(3, Cards(form).Count);

        Prompt(" 家庭 ");
        Click(form, "＋ 新增领域");
        // The name is trimmed, and the fourth card is numbered "04".
        Assert.Equal(("04", "家庭"), (Index(Cards(form)[3]), Name(Cards(form)[3])));
        WaitSaved(form);
        Assert.Equal(["工作", "健身", "阅读", "家庭"], SavedNames());
    }

    [Fact]
    public void ADomainIsRenamedAndDeletedAfterConfirming()
    {
        var form = Open("longterm");
        // The menu is taken once from the first card's name label. It is still that card's menu
        // after the rename, because the label is not replaced.
        var menu = Cards(form)[0].Controls[1].ContextMenuStrip!;
        Prompt("事业");
        menu.Items[0].PerformClick();
        Assert.Equal("事业", Name(Cards(form)[0]));
        WaitSaved(form);
        Assert.Equal(["事业", "健身", "阅读"], SavedNames());

        Confirm(DialogResult.Cancel);
        menu.Items[1].PerformClick();
        Assert.Equal(3, Cards(form).Count);
        Confirm(DialogResult.OK);
        menu.Items[1].PerformClick();
        // Once the first domain is deleted, the remaining cards are renumbered from 01.
        Assert.Equal([("01", "健身"), ("02", "阅读")], Cards(form).Select(card => (Index(card), Name(card))));
        WaitSaved(form);
        Assert.Equal(["健身", "阅读"], SavedNames());
    }
}
