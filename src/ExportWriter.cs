/*
 * Exports one week or the whole data set to a file, either as JSON through
 * DataContractJsonSerializer or as Markdown-style text saved as UTF-8 with a byte order mark.
 * WriteAll lists each domain with its non-blank goals, then every week sorted by start date. It
 * reuses AppendWeek at heading level 3 so weeks nest under its second-level section, while
 * WriteWeek starts at level 1.
 */
using System.Runtime.Serialization.Json;
using System.Text;

namespace WeekTraceV2;

internal static class ExportWriter
{
    public static void WriteWeek(string path, WeekRecord week, bool json)
    {
        if (json) { WriteJson(path, week, typeof(WeekRecord)); return; }
        var text = new StringBuilder();
        AppendWeek(text, week, 1);
        // UTF8Encoding(true) writes a byte order mark ahead of the text.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    public static void WriteAll(string path, AppData data, bool json)
    {
        if (json) { WriteJson(path, data, typeof(AppData)); return; }
        var text = new StringBuilder();
        text.AppendLine("# WEEKTRACE / 周迹").AppendLine();
        text.AppendLine($"周迹起点：{MainForm.StartOfWeek(data.Settings.WeekOne):yyyy.MM.dd}").AppendLine();
        text.AppendLine("## 长期目标");
        foreach (var domain in data.Domains)
        {
            text.AppendLine().AppendLine($"### {domain.Name}");
            if (!string.IsNullOrWhiteSpace(domain.PrimaryGoal)) text.AppendLine(domain.PrimaryGoal);
            foreach (var child in domain.ChildGoals.Where(value => !string.IsNullOrWhiteSpace(value))) text.AppendLine($"- {child}");
        }
        text.AppendLine().AppendLine("## 全部周记录");
        foreach (var week in data.Weeks.OrderBy(item => item.StartDate)) { text.AppendLine(); AppendWeek(text, week, 3); }
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    private static void WriteJson(string path, object value, Type type)
    {
        var serializer = new DataContractJsonSerializer(type);
        using var stream = File.Create(path);
        serializer.WriteObject(stream, value);
    }

    /// <summary>
    /// Headings use level, level+1 and level+2 hashes, so level 3 gives ###, #### and #####.
    /// Checklist items render as "- [x] text" or "- [ ] text", and a null output or review text
    /// becomes an empty line.
    /// </summary>
    private static void AppendWeek(StringBuilder text, WeekRecord week, int level)
    {
        var h = new string('#', level);
        var h2 = new string('#', level + 1);
        var h3 = new string('#', level + 2);
        text.AppendLine($"{h} WEEK {week.WeekNumber}").AppendLine();
        text.AppendLine($"{week.StartDate:yyyy.MM.dd}—{week.EndDate:yyyy.MM.dd}").AppendLine();
        text.AppendLine($"{h2} 周目标");
        foreach (var item in week.GoalItems) text.AppendLine($"- [{(item.IsDone ? 'x' : ' ')}] {item.Text}");
        // DayNames is indexed with the same i as DayKeys, so the two arrays are paired by
        // position.
        for (var i = 0; i < MainForm.DayKeys.Length; i++)
        {
            var day = week.GetDay(MainForm.DayKeys[i]);
            text.AppendLine().AppendLine($"{h2} {MainForm.DayNames[i]}").AppendLine();
            text.AppendLine($"{h3} 计划");
            foreach (var item in day.PlanItems) text.AppendLine($"- [{(item.IsDone ? 'x' : ' ')}] {item.Text}");
            text.AppendLine().AppendLine($"{h3} 输出").AppendLine(day.Output ?? "");
            text.AppendLine().AppendLine($"{h3} 复盘").AppendLine(day.Review ?? "");
        }
        text.AppendLine().AppendLine($"{h2} 周复盘").AppendLine(week.WeekReview ?? "");
    }
}
