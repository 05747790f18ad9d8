/*
 * Runs end-to-end checks of saving, loading, the backup copy, import of older data and export,
 * each step writing into its own subfolder of one temporary root. Run collects the names of failed
 * checks through a local callback passed to every step; an exception stops the remaining checks
 * and is recorded as one more failure. SampleWeek supplies the data for the save and export steps,
 * normalized the same way as loaded data.
 */
using System.Runtime.Serialization.Json;

namespace WeekTraceV2;

/// <summary>
/// Checks the data rules through the program's own classes in a new temporary folder, which is
/// deleted afterwards. Prints one line for each failed check; returns 0 when all pass, 1 otherwise.
/// </summary>
internal static class SelfTest
{
    public static int Run()
    {
        // A new GUID keeps the folder unique, so a store created under it starts with no saved
        // data.
        var root = Path.Combine(Path.GetTempPath(), "weektrace-selftest-" + Guid.NewGuid().ToString("N"));
        var failures = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed) failures.Add(name);
        }
        try
        {
            CheckSaveAndLoad(Path.Combine(root, "store"), Check);
            CheckLegacyImport(Path.Combine(root, "import"), Path.Combine(root, "WeekTrace"), Check);
            CheckExport(root, Check);
        }
        catch (Exception error)
        {
            failures.Add("self-test stopped: " + error.Message);
        }
        finally
        {
            // Cleanup errors are ignored so they cannot change the result.
            try { Directory.Delete(root, true); }
            catch { }
        }
        foreach (var failure in failures) Console.WriteLine("FAILED: " + failure);
        return failures.Count == 0 ? 0 : 1;
    }

    private static WeekRecord SampleWeek()
    {
        var start = MainForm.StartOfWeek(new DateTime(2026, 1, 7));
        var week = new WeekRecord { Id = start.ToString("yyyy-MM-dd"), WeekNumber = 2, StartDate = start, EndDate = start.AddDays(6), WeekReview = "周复盘内容" };
        week.GoalItems.Add(new TaskItem { Text = "读完一本书", IsDone = true });
        week.GoalItems.Add(new TaskItem { Text = "跑步三次" });
        // GetDay adds the mon day here; Normalize then adds the remaining day keys.
        var day = week.GetDay("mon");
        day.PlanItems.Add(new TaskItem { Text = "写周计划" });
        day.Output = "输出内容";
        day.Review = "复盘内容";
        week.Normalize(MainForm.DayKeys);
        return week;
    }

    private static void CheckSaveAndLoad(string folder, Action<bool, string> check)
    {
        var store = new DataStore(folder);
        var data = store.Load(MainForm.DayKeys);
        data.Weeks.Add(SampleWeek());
        check(store.Save(data), "save: " + store.LastError);
        // A second DataStore reads the file back from disk, so the checks see what was written
        // rather than the object in memory.
        var week = new DataStore(folder).Load(MainForm.DayKeys).Weeks.SingleOrDefault();
        var day = week?.GetDay("mon");
        check(week != null && week.GoalItems.Select(item => item.Text + item.IsDone).SequenceEqual(["读完一本书True", "跑步三次False"]), "goal items load back");
        check(day != null && day.PlanItems.Single().Text == "写周计划" && day.Output == "输出内容" && day.Review == "复盘内容", "day plan, output and review load back");
        check(week?.WeekReview == "周复盘内容", "week review loads back");
        var first = File.ReadAllText(Path.Combine(folder, "data.json"));
        data.Weeks[0].WeekReview = "改过";
        store.Save(data);
        // The second save must leave the exact text of the first data.json in data.backup.json.
        check(File.ReadAllText(Path.Combine(folder, "data.backup.json")) == first, "data.backup.json holds the previous save");
    }

    private static void CheckLegacyImport(string folder, string legacyFolder, Action<bool, string> check)
    {
        // The older form: goals as one multi-line string, a domain with only its text, and a day
        // saved without a plan height.
        var week = new WeekRecord { Id = "2026-01-05", WeekNumber = 2, StartDate = new DateTime(2026, 1, 5), EndDate = new DateTime(2026, 1, 11), Goals = "  第一件\r\n\r\n第二件 ##已完成##\r\n" };
        // A height of 0 is outside 150–800, so loading must reset it to 245.
        week.Days.Add(new DayRecord { Key = "mon", PlanPanelHeight = 0 });
        var legacy = new AppData { Weeks = [week], Domains = [new DomainRecord { Name = "工作", Text = "主目标\r\n\r\n子目标一\r\n子目标二" }] };
        Directory.CreateDirectory(legacyFolder);
        ExportWriter.WriteAll(Path.Combine(legacyFolder, "data.json"), legacy, true);

        // The new folder holds no data, and the test expects Load to import what was written to
        // the second folder.
        var store = new DataStore(folder, legacyFolder);
        var data = store.Load(MainForm.DayKeys);
        check(store.ImportedLegacyData && data.Settings.OnboardingSeen, "legacy data is imported and onboarding is marked seen");
        var goals = data.Weeks.Single().GoalItems;
        // Follows WeekRecord.Normalize: blank lines are dropped, texts are trimmed, and the marked
        // item loses its marker and is done.
        check(goals.Select(item => item.Text + item.IsDone).SequenceEqual(["第一件False", "第二件True"]), "legacy goals become trimmed items, the marked one done");
        var domain = data.Domains.Single();
        check(domain.PrimaryGoal == "主目标" && domain.ChildGoals.SequenceEqual(["子目标一", "子目标二"]), "legacy domain text becomes primary and child goals");
        check(data.Weeks.Single().GetDay("mon").PlanPanelHeight == 245, "legacy plan height 0 becomes 245");
        check(File.Exists(Path.Combine(folder, "data.v1-import.json")), "data.v1-import.json is kept");
    }

    private static void CheckExport(string folder, Action<bool, string> check)
    {
        var week = SampleWeek();
        var markdownPath = Path.Combine(folder, "week.md");
        ExportWriter.WriteWeek(markdownPath, week, false);
        var markdown = File.ReadAllLines(markdownPath);
        string[] headings = ["# WEEK 2", "## 周目标", .. MainForm.DayNames.Select(name => "## " + name), "## 周复盘", "- [x] 读完一本书", "- [ ] 跑步三次"];
        foreach (var heading in headings) check(markdown.Contains(heading), "Markdown export has " + heading);

        var jsonPath = Path.Combine(folder, "week.json");
        ExportWriter.WriteWeek(jsonPath, week, true);
        using var stream = File.OpenRead(jsonPath);
        // Read with the serializer directly rather than through DataStore, so the exported file
        // must be a plain WeekRecord contract.
        var read = (WeekRecord)new DataContractJsonSerializer(typeof(WeekRecord)).ReadObject(stream);
        // Item ids are compared too, so export must keep each item's id.
        check(read.WeekNumber == week.WeekNumber && read.StartDate == week.StartDate && read.WeekReview == week.WeekReview
            && read.GoalItems.Select(item => item.Id + item.Text + item.IsDone).SequenceEqual(week.GoalItems.Select(item => item.Id + item.Text + item.IsDone))
            && read.GetDay("mon").Output == "输出内容" && read.GetDay("mon").PlanItems.Single().Text == "写周计划", "JSON export reads back as the same week");
    }
}
