// Stand-in for the NAPS2.Sdk package (NAPS2.Pdf), which the registry here does not serve: PdfExporter writes the
// scanned images to a PDF through PDFsharp, one page an image, sized from its pixels at the scan's resolution.
using NAPS2.Images;
using NAPS2.Scan;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace NAPS2.Pdf;

public sealed class PdfExporter
{
    public PdfExporter(ScanningContext scanningContext)
    {
    }

    public Task<bool> Export(string path, ICollection<ProcessedImage> images) => Task.Run(() =>
    {
        using var document = new PdfDocument();
        foreach (var image in images)
        {
            using var picture = XImage.FromFile(image.ImagePath);
            var dpi = image.Dpi > 0 ? image.Dpi : 72;
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(picture.PixelWidth * 72.0 / dpi);
            page.Height = XUnit.FromPoint(picture.PixelHeight * 72.0 / dpi);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(picture, 0, 0, page.Width.Point, page.Height.Point);
        }

        document.Save(path);
        return images.Count > 0;
    });
}
