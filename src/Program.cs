/*
 * Picks a run mode from the command-line flags, checked in this order: "--self-test" runs SelfTest
 * and uses its result as the exit code, "--export-menu-test" exercises MainForm's export menu,
 * "--screenshot" with "--screen weekone" saves a PNG of WeekOneForm, and otherwise MainForm opens
 * normally. Each test or capture mode closes its form after it is shown, so Application.Run
 * returns.
 */
namespace WeekTraceV2;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            Environment.ExitCode = SelfTest.Run();
            return;
        }

        var shot = Array.IndexOf(args, "--screenshot");
        var screenIndex = Array.IndexOf(args, "--screen");
        // "--screen" takes the next argument as its value; if the flag is absent or last, screen
        // stays null.
        var screen = screenIndex >= 0 && screenIndex + 1 < args.Length ? args[screenIndex + 1] : null;
        if (args.Contains("--export-menu-test", StringComparer.OrdinalIgnoreCase))
        {
            var testForm = new MainForm(screenshotMode: true, startScreen: "week");
            // BeginInvoke runs the test after the Shown handler returns, so it acts on a form that
            // is already displayed.
            testForm.Shown += (_, _) => testForm.BeginInvoke(() =>
            {
                try
                {
                    testForm.ExerciseExportMenuForTest();
                    Environment.ExitCode = 0;
                }
                catch
                {
                    // An exception from the menu exercise gives exit code 1.
                    Environment.ExitCode = 1;
                }
                finally
                {
                    testForm.Close();
                }
            });
            Application.Run(testForm);
            return;
        }
        // Capture needs a path right after "--screenshot"; without one, this branch is skipped.
        if (shot >= 0 && shot + 1 < args.Length && string.Equals(screen, "weekone", StringComparison.OrdinalIgnoreCase))
        {
            var outputPath = Path.GetFullPath(args[shot + 1]);
            var dialog = new WeekOneForm(MainForm.StartOfWeek(DateTime.Today));
            dialog.Shown += (_, _) => dialog.BeginInvoke(() =>
            {
                using var bitmap = new Bitmap(dialog.Width, dialog.Height);
                dialog.DrawToBitmap(bitmap, new Rectangle(Point.Empty, dialog.Size));
                bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                dialog.Close();
            });
            Application.Run(dialog);
            return;
        }
        var form = new MainForm(screenshotMode: shot >= 0, startScreen: screen);
        // screenshotMode is set whenever "--screenshot" is present, but the image is only saved
        // when a path follows the flag.
        if (shot >= 0 && shot + 1 < args.Length)
        {
            var outputPath = Path.GetFullPath(args[shot + 1]);
            form.Shown += (_, _) => form.BeginInvoke(() =>
            {
                using var bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                form.Close();
            });
        }
        Application.Run(form);
    }
}
