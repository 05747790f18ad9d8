/*
 * Tests the data side of the program, partly through the main window and partly on DataStore
 * directly. They cover renumbering weeks from a chosen WEEK 1, Ctrl+S and the export menu,
 * recovery from an unreadable data file, the hashed snapshot made when the stored version differs,
 * and skipping a legacy folder that names the data folder. Each dialog reply is queued with Answer
 * before the click that opens the modal dialog, because the reply can only run inside that
 * dialog's loop.
 */
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace WeekTraceV2.Tests;

public class DataTests : UiTest
{
    /// <summary>
    /// Must be called before the click that opens the dialog. It sets the picker and presses the
    /// dialog's AcceptButton, so the form's Value is read as if the user had confirmed.
    /// </summary>
    private static void PickWeekOne(DateTime date) => Answer(dialog => dialog is WeekOneForm, dialog =>
    {
        Find<DateTimePicker>(dialog).Value = date;
        ((Button)dialog.AcceptButton!).PerformClick();
    });

    [Fact]
    public void WeekOneRenumbersEveryWeekUnlessTheSameWeekIsPicked()
    {
        var form = Open();
        // Later asserts read this same label object, so the header has to be updated in place for
        // them to see the new text.
        var header = Find<Label>(form, label => label.Text.StartsWith("WEEK"));
        var before = header.Text;
        // The data file's write time is the proof that nothing was saved: if the first pick is a
        // no-op, both the header text and this timestamp stay as they were.
        var written = File.GetLastWriteTimeUtc(DataFile);
        PickWeekOne(new DateTime(2025, 12, 31));
        Click(form, "周迹起点");
        Assert.Equal(before, header.Text);
        Assert.Equal(written, File.GetLastWriteTimeUtc(DataFile));

        // Picking the Thursday of the week two weeks before this one: WEEK 1 is stored as that
        // week's Monday, the next week is WEEK 2, and the current week becomes WEEK 3, both in the
        // header and on a button.
        var monday = MainForm.StartOfWeek(DateTime.Today).AddDays(-14);
        PickWeekOne(monday.AddDays(3));
        Click(form, "周迹起点");
        Assert.Equal("WEEK 3", header.Text);
        Assert.Contains(All(form).OfType<Button>(), button => button.Text == "WEEK 3");
        var saved = Saved();
        Assert.Equal(monday, saved.Settings.WeekOne);
        // Only the current week has a record, so Single() checks both that its number was
        // rewritten and that no extra week was added.
        Assert.Equal(3, saved.Weeks.Single().WeekNumber);
    }

    [Fact]
    public void ExportWritesMarkdownOrJsonByTheChosenNameAndCtrlSSaves()
    {
        var form = Open();
        Click(form, "＋ 新增一行");
        Find<GoalRow>(form).Controls.OfType<TextBox>().Single().Text = "导出目标";
        // Ctrl+S saves at once, so the goal is on disk without waiting for the save timer.
        Key(form, Keys.Control | Keys.S);
        Assert.Equal("导出目标", Saved().Weeks.Single().GoalItems.Single().Text);

        // The private export menu is read by reflection so that its items can be clicked directly
        // after Ctrl+E.
        var menu = Field<ContextMenuStrip>(form, "_exportMenu");
        // Queues a reply for either export dialog. The reply types a full path into the editable
        // (DropDown) combo box and presses Save. Then Ctrl+E and the given menu item open that
        // dialog. Item 0 exports the current week, item 1 exports everything.
        void Export(int item, string name)
        {
            Answer(dialog => dialog.Text is "导出当前周记录" or "导出全部记录", dialog =>
            {
                Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = Path.Combine(Home, name);
                Click(dialog, "Save");
            });
            Key(form, Keys.Control | Keys.E);
            menu.Items[item].PerformClick();
        }
        Export(0, "week.md");
        var markdown = File.ReadAllText(Path.Combine(Home, "week.md"));
        // The Markdown starts with the week heading and writes an unticked goal as a "- [ ]" list
        // item.
        Assert.StartsWith("# WEEK", markdown);
        Assert.Contains("- [ ] 导出目标", markdown);

        Export(1, "all.json");
        using var stream = File.OpenRead(Path.Combine(Home, "all.json"));
        // The JSON export has to deserialize back into AppData, so it uses the same data contract
        // as the store.
        var all = (AppData)new DataContractJsonSerializer(typeof(AppData)).ReadObject(stream);
        Assert.Equal("导出目标", all.Weeks.Single().GoalItems.Single().Text);
        // The three default domains are exported along with the week.
        Assert.Equal(3, all.Domains.Count);
    }

    [Fact]
    public void AnUnreadableDataFileGivesItsBackupOrElseTheDefaultData()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(DataFile, "{ not json");
        var store = new DataStore(DataFolder);
        // With garbage in data.json and no backup yet, Load falls back to the default three
        // domains and no weeks, and it does not count this as a legacy import.
        var data = store.Load(MainForm.DayKeys);
        Assert.Equal(["工作", "健身", "阅读"], data.Domains.Select(domain => domain.Name));
        Assert.Empty(data.Weeks);
        Assert.False(store.ImportedLegacyData);

        // With a readable backup, its data is loaded and outlasts the saves of a start and a close.
        ExportWriter.WriteAll(Path.Combine(DataFolder, "data.backup.json"), new AppData { Domains = [new DomainRecord { Name = "备份" }] }, true);
        // Opening and closing the window both save. The backup's single domain must still be what
        // a fresh store reads afterwards.
        Open().Close();
        Assert.Equal(["备份"], Saved().Domains.Select(domain => domain.Name));
    }

    [Fact]
    public void AnUnknownVersionMakesASnapshotWithHashes()
    {
        var store = new DataStore(DataFolder);
        // Saving first creates a real data.json, so the snapshot has it to copy and hash.
        store.Save(store.Load(MainForm.DayKeys));
        File.WriteAllText(Path.Combine(DataFolder, "data.v1-import.json"), "{}");
        // A stored version that differs from the running assembly's version is what triggers the
        // snapshot on the next Load.
        File.WriteAllText(Path.Combine(DataFolder, "current.version"), "0.0.1");
        new DataStore(DataFolder).Load(MainForm.DayKeys);

        var snapshot = Directory.GetDirectories(Path.Combine(DataFolder, "版本备份")).Single();
        // The snapshot folder name begins with the running version in major.minor.build form.
        Assert.StartsWith("升级至V" + typeof(DataStore).Assembly.GetName().Version!.ToString(3) + "前_", Path.GetFileName(snapshot));
        var hashes = File.ReadAllLines(Path.Combine(snapshot, "SHA256.txt"));
        // Each line holds the hash first. The file name is everything after the second space, so
        // split with a limit of 3 the name is the third part. Both data files are listed,
        // data.json first.
        Assert.Equal(["data.json", "data.v1-import.json"], hashes.Select(line => line.Split([' '], 3)[2]));
        using var sha = SHA256.Create();
        foreach (var line in hashes)
            Assert.Equal(line.Split(' ')[0], BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(DataFolder, line.Split([' '], 3)[2])))).Replace("-", ""));
        // After the snapshot, current.version holds the running version, so the next Load makes no
        // new snapshot.
        Assert.Equal(typeof(DataStore).Assembly.GetName().Version!.ToString(3), File.ReadAllText(Path.Combine(DataFolder, "current.version")));
    }

    [Fact]
    public void ALegacyFolderThatIsTheDataFolderIsSkipped()
    {
        // The folders' names differ only in case, which the store takes as the same folder.
        var legacy = Path.Combine(Home, "DATA");
        Directory.CreateDirectory(legacy);
        ExportWriter.WriteAll(Path.Combine(legacy, "data.json"), new AppData { Domains = [new DomainRecord { Name = "旧" }] }, true);
        // The data folder is given in lower case and the legacy folder in upper case.
        var store = new DataStore(Path.Combine(Home, "data"), legacy);
        // Three default domains mean the legacy data.json was not imported.
        Assert.Equal(3, store.Load(MainForm.DayKeys).Domains.Count);
        Assert.False(store.ImportedLegacyData);

        // With a data folder that really differs, the same legacy file is imported and its single
        // domain replaces the defaults.
        var other = new DataStore(Path.Combine(Home, "other"), legacy);
        Assert.Equal("旧", other.Load(MainForm.DayKeys).Domains.Single().Name);
    }
}
