// Stand-in for the scanner device itself (no scanner here). Its sheets come from the folder named by the environment
// variable SCANNER_STANDIN_DIR: each subfolder is one device, named after the folder, answering through WIA; each
// PNG or JPEG in it is one sheet, in file-name order. Flatbed scans the first sheet, Feeder all of them.
// With the variable unset or no subfolder, no device is found.
using NAPS2.Scan;

namespace NAPS2;

internal static class StandInScanner
{
    private static readonly string[] SheetExtensions = [".png", ".jpg", ".jpeg"];

    private static string? Root => Environment.GetEnvironmentVariable("SCANNER_STANDIN_DIR");

    public static List<ScanDevice> ListDevices(Driver driver)
    {
        var root = Root;
        if (driver != Driver.Wia || string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return [];
        }

        return Directory.GetDirectories(root)
            .OrderBy(folder => folder, StringComparer.Ordinal)
            .Select(folder => new ScanDevice(driver, Path.GetFileName(folder), Path.GetFileName(folder)))
            .ToList();
    }

    public static IEnumerable<string> FeedSheets(ScanDevice device, PaperSource paperSource)
    {
        var folder = Path.Combine(Root ?? string.Empty, device.ID);
        var sheets = Directory.GetFiles(folder)
            .Where(file => SheetExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
            .OrderBy(file => Path.GetFileName(file), StringComparer.Ordinal);
        return paperSource == PaperSource.Flatbed ? sheets.Take(1) : sheets;
    }
}
