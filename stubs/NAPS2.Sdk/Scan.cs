// Stand-in for the NAPS2.Sdk package (NAPS2.Scan), which the registry here does not serve: only the members that
// ScannerSelectForm and ScannerService call. The devices and their sheets come from StandInScanner.
using NAPS2.Images;

namespace NAPS2.Scan;

public enum Driver
{
    Wia,
    Twain,
}

public enum PaperSource
{
    Flatbed,
    Feeder,
}

public sealed class ScanDevice
{
    public ScanDevice(Driver driver, string id, string name)
    {
        Driver = driver;
        ID = id;
        Name = name;
    }

    public Driver Driver { get; }
    public string ID { get; }
    public string Name { get; }
}

public sealed class ScanOptions
{
    public ScanDevice? Device { get; set; }
    public int Dpi { get; set; }
    public BitDepth BitDepth { get; set; }
    public PaperSource PaperSource { get; set; }
    public bool UseNativeUI { get; set; }
    public IntPtr DialogParent { get; set; }
    public PageSize? PageSize { get; set; }
    public bool MaxQuality { get; set; }
    public int Quality { get; set; }
}

public sealed class ScanningContext : IDisposable
{
    public ScanningContext(ImageContext imageContext)
    {
    }

    public void Dispose()
    {
    }
}

public sealed class ScanController
{
    public ScanController(ScanningContext scanningContext)
    {
    }

    public Task<List<ScanDevice>> GetDeviceList(Driver driver) =>
        Task.Run(() => StandInScanner.ListDevices(driver));

    /// <summary>
    /// This stub reads only Device, PaperSource and Dpi and ignores other options such as BitDepth,
    /// PageSize and UseNativeUI, which NAPS2 applies to the scan.
    /// </summary>
    public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options)
    {
        foreach (var sheet in StandInScanner.FeedSheets(options.Device!, options.PaperSource))
        {
            await Task.Yield();
            yield return new ProcessedImage(sheet, options.Dpi);
        }
    }
}
