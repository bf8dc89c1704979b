/*
 * Starts the Windows Forms app and opens the main window only if the license check passes.
 */
namespace TipificadorPDF;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        var licenseGate = new LicenseGate();
        if (!licenseGate.EnsureLicensed())
        {
            return;
        }

        Application.Run(new MainForm());
    }
}
