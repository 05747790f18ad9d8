/*
 * The shared base for UI tests. It opens a MainForm, reads saved data through a fresh DataStore,
 * walks the control tree, answers modal dialogs from timers, calls protected Control handlers by
 * reflection, and drives drags with the real pointer. Parallel runs are disabled because the
 * environment variable, Application.OpenForms and the pointer are shared by the whole process.
 */
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeekTraceV2.Tests;

/// <summary>
/// Each test gets its own data folder: LocalApplicationData is $XDG_DATA_HOME under Mono, so the
/// program's default DataStore writes into a temporary folder, never the real one.
/// </summary>
public abstract class UiTest : IDisposable
{
    /// <summary>
    /// A new GUID per test instance, so no two tests share data.
    /// </summary>
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "weektrace-test-" + Guid.NewGuid().ToString("N"));
    protected string DataFolder => Path.Combine(Home, "WeekTraceV2");
    protected string DataFile => Path.Combine(DataFolder, "data.json");

    protected UiTest()
    {
        Directory.CreateDirectory(Home);
        // Set before any form or store is created, so the program's default data folder resolves
        // under Home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    public void Dispose()
    {
        // Forms are closed before the folder is deleted, since closing can save. The list is
        // copied because closing changes OpenForms.
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
        Directory.Delete(Home, true);
    }

    internal static MainForm Open(string? screen = null, bool screenshotMode = false)
    {
        var form = new MainForm(screenshotMode, screen);
        form.Show();
        // Processes pending messages so the form has finished showing before the test touches it.
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// A fresh store reads what is on disk, so only data that was really saved is seen.
    /// </summary>
    internal AppData Saved() => new DataStore(DataFolder).Load(MainForm.DayKeys);

    /// <summary>
    /// Depth-first: each control comes before its own children.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>
    /// Throws if nothing matches, which fails the test.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(control => match?.Invoke(control) ?? true);

    internal static Control? Page(Form form) => All(form).FirstOrDefault(control => control is WeeklyTaskPage or DailyPage or WeekReviewPage or LongTermPage);

    /// <summary>
    /// Hidden buttons are skipped, so a button with the same text on a hidden panel is not pressed.
    /// </summary>
    internal static void Click(Control root, string text) => Find<Button>(root, button => button.Text == text && button.Visible).PerformClick();

    internal static void WaitFor(Func<bool> condition)
    {
        // Pumps messages for up to 5 seconds, then asserts, so a condition that never holds fails
        // instead of hanging.
        var until = DateTime.Now.AddSeconds(5);
        while (!condition() && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    /// <summary>Waits for the 500 ms save timer: SAVING, then SAVED.</summary>
    internal static void WaitSaved(Form form)
    {
        // Must be called right after an edit: SAVING has to show before the timer fires.
        Assert.Equal("SAVING", Find<Label>(form, label => label.Text.StartsWith("SAV")).Text);
        WaitFor(() => All(form).OfType<Label>().Any(label => label.Text == "SAVED"));
    }

    /// <summary>Answers the next modal dialog that matches, from a timer that runs inside its loop.</summary>
    internal static void Answer(Func<Form, bool> match, Action<Form> answer)
    {
        // A WinForms timer ticks on the UI message loop, which a modal dialog keeps running. So it
        // must be started before the call that shows the dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
            // Matching dialogs that are not yet shown are skipped until a later tick.
            if (dialog is null || !dialog.Visible) return;
            // Disposing first stops further ticks, so the answer runs exactly once even if it
            // opens another dialog.
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// The overload is picked by the runtime types of the arguments among Control's non-public
    /// instance methods. The null-forgiving ! means a wrong name or argument type fails here.
    /// </summary>
    internal static void Call(Control control, string method, params object[] args) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, args.Select(arg => arg.GetType()).ToArray(), null)!.Invoke(control, args);

    internal static void Key(Form form, Keys keys) => Call(form, "OnKeyDown", new KeyEventArgs(keys));

    /// <summary>Presses the left button on a control, moves the real pointer to screenY and releases.</summary>
    internal static void Drag(Control control, int screenY)
    {
        // The pointer is placed at the control's centre before the press. The event arguments
        // carry zero coordinates, so movement is seen only through the real pointer position.
        var start = control.PointToScreen(new Point(control.Width / 2, control.Height / 2));
        Cursor.Position = start;
        Call(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        Cursor.Position = new Point(start.X, screenY);
        // Waits until the system reports the new pointer position before sending the move and the
        // release.
        WaitFor(() => Control.MousePosition.Y == screenY);
        Call(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
        Call(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
    }

    /// <summary>
    /// Looks the field up on the target's runtime type only, by its exact name.
    /// </summary>
    internal static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);
}
