namespace VelviVel;

/// <summary>
/// The start-up settings that the .NET 6+ Windows Forms generator would write, for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
