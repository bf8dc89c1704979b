/*
 * Lists WIA devices and then TWAIN devices through one scanning context, and identifies each
 * device by a "driver|ID" string. Each scanned image becomes its own PDF in the scan temp folder,
 * and its path is handed back as the page arrives. The context is shared by the controller and the
 * exporter and is released on Dispose.
 */
using NAPS2.Images.Gdi;
using NAPS2.Pdf;
using NAPS2.Scan;
using TipificadorPDF.Core.Configuration;

namespace TipificadorPDF.Scanning;

/// <summary>
/// Escáneres instalados (WIA y TWAIN) y digitalización página a página hacia PDF temporales.
/// </summary>
public sealed class ScannerService : IDisposable
{
    private readonly ScanningContext _scanningContext = new(new GdiImageContext());
    private readonly ScanController _controller;

    public ScannerService()
    {
        _controller = new ScanController(_scanningContext);
    }

    public async Task<IReadOnlyList<ScanDevice>> GetDevicesAsync()
    {
        var devices = new List<ScanDevice>();
        foreach (var driver in new[] { Driver.Wia, Driver.Twain })
        {
            devices.AddRange(await _controller.GetDeviceList(driver));
        }

        return devices;
    }

    /// <summary>
    /// Includes the driver so that the same ID under WIA and under TWAIN stays distinct.
    /// </summary>
    public static string FormatDeviceKey(ScanDevice device) => $"{device.Driver}|{device.ID}";

    public ScanDevice? FindDevice(IReadOnlyList<ScanDevice> devices, string? key) =>
        string.IsNullOrWhiteSpace(key) ? null : devices.FirstOrDefault(d => FormatDeviceKey(d) == key);

    /// <summary>
    /// Lazy: no folder is created and no scan starts until the caller begins enumerating.
    /// </summary>
    public async IAsyncEnumerable<string> ScanToTempPdfPathsAsync(ScanDevice device, ScanOptions options)
    {
        Directory.CreateDirectory(AppPaths.ScanTempDirectory);
        var exporter = new PdfExporter(_scanningContext);

        await foreach (var image in _controller.Scan(options))
        {
            // Each image is disposed once the caller asks for the next path or stops enumerating.
            using (image)
            {
                // The timestamp plus a GUID keeps names unique when several pages arrive in the
                // same second.
                var path = Path.Combine(AppPaths.ScanTempDirectory, $"escaneo_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.pdf");
                await exporter.Export(path, [image]);
                yield return path;
            }
        }
    }

    public void Dispose() => _scanningContext.Dispose();
}
