namespace TipificadorPDF;

/// <summary>Lo que el generador de WinForms de .NET 6+ produce y net48 no trae.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or it throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
