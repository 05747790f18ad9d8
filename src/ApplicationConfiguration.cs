namespace WeekTraceV2;

/// <summary>
/// The start-up settings that newer SDKs generate for Windows Forms; net48 needs them written out.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
