/*
 * User settings with their defaults. Clone copies each document type individually, so editing a
 * type in the clone does not change the original.
 */
namespace TipificadorPDF.Core.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Stored unexpanded; PathExpander.Expand resolves the %USERPROFILE% token.
    /// </summary>
    public string OutputBaseFolder { get; set; } = @"%USERPROFILE%\Documents\SALIDA";
    /// <summary>
    /// When passed as splitMaxSizeMb to PdfExportService.Export, zero or a negative value disables
    /// splitting.
    /// </summary>
    public int SplitMaxSizeMb { get; set; } = 100;
    public string LastInvoicePrefix { get; set; } = string.Empty;
    public int ThumbnailStripHeight { get; set; } = 280;

    /// <summary>
    /// Última versión cuyo mensaje de actualización fue descartado por el usuario.
    /// </summary>
    public string? DismissedUpdateVersion { get; set; }

    public string? LastScannerDeviceKey { get; set; }

    public List<DocumentType> DocumentTypes { get; set; } = DefaultDocumentTypes.Create();

    public AppSettings Clone()
    {
        return new AppSettings
        {
            OutputBaseFolder = OutputBaseFolder,
            SplitMaxSizeMb = SplitMaxSizeMb,
            LastInvoicePrefix = LastInvoicePrefix,
            ThumbnailStripHeight = ThumbnailStripHeight,
            DismissedUpdateVersion = DismissedUpdateVersion,
            LastScannerDeviceKey = LastScannerDeviceKey,
            DocumentTypes = DocumentTypes.Select(t => t.Clone()).ToList()
        };
    }
}
