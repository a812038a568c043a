/// <summary>
/// Enables visual styles and GDI-based text rendering for Windows Forms controls.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
