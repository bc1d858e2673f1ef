namespace Zalrato.Launcher;

/// <summary>Was der Windows-Forms-Generator von .NET ausgibt, soweit net48 es kennt.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
